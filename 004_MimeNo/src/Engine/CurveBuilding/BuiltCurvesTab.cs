/*
 * Converts the run's latest curve builds into flat sheet rows and applies such rows back to a run
 * as supplied curves. FromRun walks the regimes in CurveBuildInputs.Regimes order. It groups each
 * build's points into one BuiltCurveRow per curve, and Row cleans and sorts each row's nodes. When
 * rows are read back, Check validates each one and Identity gives a valid row a key that does not
 * depend on spelling. ApplyAsSupplied keeps only the rows that pass Check and hands each regime's
 * rows to ApplySolvencyIi, ApplyIcs, ApplyBermuda or ApplyRegimeCurves. Those methods replace the
 * run's curves of the same identity and return notes. Check, Identity and the Apply methods share
 * the same Try helpers and Normalize, so a row that passes Check parses to the same values
 * everywhere.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using MimeNo.Engine.Ics;
using MimeNo.Models;

namespace MimeNo.Engine.CurveBuilding;

/// <summary>
/// The interchange block the Curve builder writes to a workbook (its <c>BuiltCurves</c>
/// sheet) and the SCR Calculator reads back in as pasted curves.
///
/// One row is one curve; the columns that do not apply to its regime are left blank:
/// Solvency II is keyed by basis, currency, curve type and scenario, ICS by currency,
/// curve type, bucket, curve set and basis, Bermuda by currency and scenario, and the
/// other regimes by currency or region and curve type.
/// </summary>
public static class BuiltCurvesTab
{
    /// <summary>
    /// The worksheet's name, and the title text that goes with the block.
    /// </summary>
    public const string SheetName   = "BuiltCurves";
    public const string Title       = "SCR Calculator — curves from the Curve builder";

    /// <summary>Header of the Regime column (<see cref="RegimeLabel"/>).</summary>
    public const string HeaderRegime = "Regime";
    /// <summary>Header of the Key column: the currency or the region.</summary>
    public const string HeaderKey       = "Key";
    /// <summary>
    /// Header of the curve type column; FromRun leaves it blank on Bermuda rows, whose curves are
    /// told apart by Scenario instead.
    /// </summary>
    public const string HeaderCurveType = "CurveType";
    /// <summary>S2: Base, Up or Down; Bermuda: the curve's scenario.</summary>
    public const string HeaderScenario  = "Scenario";
    /// <summary>ICS: the liability bucket.</summary>
    public const string HeaderBucket    = "Bucket";
    /// <summary>ICS: the curve set the pasted curve belongs to.</summary>
    public const string HeaderCurveSet  = "CurveSet";
    /// <summary>S2: the curve basis (blank: EUPostReform); ICS: "" (the ICS), ESR, KICS or TWICS.</summary>
    public const string HeaderBasis     = "Basis";
    /// <summary>The date the curve is as of.</summary>
    public const string HeaderAsOfDate  = "AsOfDate";
    /// <summary>Where the curve was built from (free text, e.g. "Curve builder: ICS built 2026-05-29").</summary>
    public const string HeaderSource    = "Source";

    /// <summary>The key columns of a row, in sheet order.</summary>
    public static IReadOnlyList<string> KeyHeaders { get; } =
    [
        HeaderRegime, HeaderKey, HeaderCurveType, HeaderScenario, HeaderBucket,
        HeaderCurveSet, HeaderBasis, HeaderAsOfDate, HeaderSource,
    ];

    /// <summary>The label of the regime in the Regime column.</summary>
    public static string RegimeLabel(CurveBuildRegime regime) => CurveSources.RegimeLabel(regime);

    /// <summary>The regime a Regime cell names, or nothing for an empty cell or a name
    /// with no regime this writes.</summary>
    public static CurveBuildRegime? ParseRegime(string? text)
    {
        // Drops every character that is not a letter or digit and uppercases the rest, so
        // "Solvency II", "solvency-ii" and "SOLVENCY_II" all become "SOLVENCYII"; a null cell
        // becomes an empty key.
        var key = new string((text ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        // Only the three regimes with their own sheets are matched on the stripped key. Any other
        // text goes, unstripped, to RegimeCurveRegimes.Normalize and is matched on its result; a
        // text that matches neither gives null.
        return key switch
        {
            "SOLVENCYII" or "SOLVENCYUK" or "SOLVENCY2" or "ALVIRIO" or "S2" => CurveBuildRegime.SolvencyII,
            "ICS" or "INSURANCECAPITALSTANDARD"                          => CurveBuildRegime.Ics,
            "BMA" or "BERMUDA" or "BSCR" or "BERMUDABSCR"                => CurveBuildRegime.Bermuda,
            _ => RegimeCurveRegimes.Normalize(text) switch
            {
                "LICAT"  => CurveBuildRegime.Licat,
                "MCT"    => CurveBuildRegime.Mct,
                "NAIC"   => CurveBuildRegime.Naic,
                "CROSS"  => CurveBuildRegime.Cross,
                "LAGIC"  => CurveBuildRegime.Lagic,
                "HKRBC"  => CurveBuildRegime.HkRbc,
                "SGRBC"  => CurveBuildRegime.SgRbc,
                "SST"    => CurveBuildRegime.Sst,
                "SAM"    => CurveBuildRegime.Sam,
                _        => (CurveBuildRegime?)null,
            },
        };
    }

    /// <summary>The workbook sheet the regime's curves are read from when the builder
    /// has none for it.</summary>
    public static string SuppliedTable(CurveBuildRegime regime) => regime switch
    {
        CurveBuildRegime.SolvencyII => "S2Curves",
        CurveBuildRegime.Ics        => "ICSCurves",
        CurveBuildRegime.Bermuda    => "the curve section of the BMA tab",
        _ => $"the {RegimeCurveRegimes.Normalize(CurveBuildSelection.RegimeName(regime))} rows of RegimeCurves; without them, the run's risk-free curves",
    };

    /// <summary>What a pasted curve of the regime replaces — the configuration-supplied curve of
    /// the same identity.</summary>
    public static string Replaces(CurveBuildRegime regime) => regime switch
    {
        CurveBuildRegime.SolvencyII =>
            "The S2Curves curves of the same basis, currency and curve type, when the sheet has its " +
            "Base curve (Base, Up and Down; an Up or Down the sheet " +
            "does not have is generated from its Base by the curve generator).",
        CurveBuildRegime.Ics =>
            "The ICSCurves curves of the same currency, curve type, bucket, curve set and basis " +
            "(Basis ESR: a Japan ESR curve; Basis KICS: a Korea K-ICS curve; Basis TWICS: a Taiwan TW-ICS curve).",
        CurveBuildRegime.Bermuda =>
            "The BMA curves of the same currency — all four scenarios (Base, InterestUp, InterestDown, StandardApproach).",
        CurveBuildRegime.Licat =>
            "The RegimeCurves LICAT curves of the same region (RiskFree and Spread).",
        _ => $"The RegimeCurves {RegimeCurveRegimes.Normalize(CurveBuildSelection.RegimeName(regime))} curves of the same currency " +
             $"(every curve type: {string.Join(", ", RegimeCurveTypes.For(CurveBuildSelection.RegimeName(regime)))}).",
    };

    /// <summary>The calculations the regime's curves are used in (or, for LICAT, the curves
    /// the Spread rows are computed from).</summary>
    public static string UsedFor(CurveBuildRegime regime) => regime switch
    {
        CurveBuildRegime.SolvencyII =>
            "RFR: the valuation and interest rate risk of every asset, liability and derivative in the currency; RFRVA: the " +
            "liabilities that take the volatility adjustment. Used when the workbook's Solvency II curve basis " +
            "(its Regime setting) is the curves' basis (EUPostReform).",
        CurveBuildRegime.Ics =>
            "RFR and its stresses: the ICS interest rate risk of assets and liabilities; Relevant, Valuation, NDSR and Interest curves: the " +
            "liabilities of their bucket (and of the portfolio named in CurveSet).",
        CurveBuildRegime.Bermuda =>
            "Base, InterestUp and InterestDown: the BSCR interest rate risk of assets and " +
            "liabilities; StandardApproach: the liabilities when LiabilityDiscountCurve is " +
            "StandardApproach.",
        CurveBuildRegime.Licat =>
            "RiskFree: the run's risk-free curve of the region's currency; Spread: 90% of it is added to the " +
            "liability discount rate to year 20.",
        CurveBuildRegime.Mct =>
            "RiskFree: shocked by ±1.25% for assets and liabilities; Discount: the insurance liabilities (shocked " +
            "risk-free plus Discount − RiskFree).",
        CurveBuildRegime.Naic =>
            "Valuation: the statutory reserve of a liability without NAIC_StatutoryReserve; " +
            "Treasury: for information.",
        CurveBuildRegime.Cross =>
            "Valuation: the life insurance risk shocks; RiskFree, Discount, AdverseUp and AdverseDown: the interest rate risk of a life insurer.",
        CurveBuildRegime.Lagic =>
            "RiskFree: the interest rate and inflation stresses and the life stresses; Discount: the annuity blocks' " +
            "illiquidity premium (Discount − RiskFree) unless the IlliquidityPremium item is entered.",
        CurveBuildRegime.HkRbc =>
            "RiskFree: the interest rate risk revaluation of assets and liabilities, the life stresses and, with " +
            "CurrentEstimateBasis Specified curve, the current estimates (each with the block's matching adjustment); " +
            "AdverseUp and AdverseDown: the r.47 interest rate risk scenarios (without them, the r.47 relative shocks on RiskFree).",
        CurveBuildRegime.Sst =>
            "RiskFree: the SST balance sheet (insurance cash flows, fixed-income rows with their implied spreads), the market model's initial rates " +
            "(ln(1 + r)) and the MVM discounting; JPY without a curve uses the USD curve.",
        CurveBuildRegime.Sam =>
            "RiskFree: the nominal PA Government Bond Curve — the FSI 4.1 nominal interest rate shocks on assets and liabilities, the life stresses, the " +
            "one-year rate of the risk margin and, with ValuationBasis Prescribed curve, the best estimates; " +
            "Real: the real curve the real interest rate shocks move (inflation-linked items; without it, the nominal curve less the ExpectedInflation item).",
        CurveBuildRegime.SgRbc =>
            "RiskFree: the interest rate mismatch revaluation of assets and liabilities (the Table 4E adjustments applied by the engine, the IP or MA added " +
            "for the liabilities), the life stresses and, with " +
            "ValuationBasis Prescribed curve, the policy liabilities; " +
            "AdverseUp and AdverseDown, when supplied with RiskFree: the interest rate scenarios " +
            "in place of the Table 4E adjustments.",
        _ => string.Empty,
    };

    /// <summary>The curves of the run's last curve builds, one row per curve. A regime whose
    /// last build has no curves, or has errors (bar Solvency II and ICS, which keep the curves
    /// they completed), contributes none and is reported through <paramref name="skipped"/>.</summary>
    public static IReadOnlyList<BuiltCurveRow> FromRun(RunModel run, List<string>? skipped = null)
    {
        // Rows come out grouped by regime in CurveBuildInputs.Regimes order and, within a regime,
        // in the order set by that regime's OrderBy chain.
        System.ArgumentNullException.ThrowIfNull(run);

        // Writes a new CurveBuildInputs into the run when it has none, so reading the rows can
        // change the run; the loop below then never reads from a null.
        run.CurveBuild ??= new CurveBuildInputs();
        var rows = new List<BuiltCurveRow>();
        foreach (var regime in CurveBuildInputs.Regimes)
        {
            var inputs = run.CurveBuild.Get(regime);
            var result = inputs.Result;
            // A regime that was never built has no result; it is passed over without a note in
            // skipped.
            if (result is null)
            {
                continue;
            }
            // A Solvency II or ICS build with errors keeps the curves it completed.
            var partialBuild = regime is CurveBuildRegime.SolvencyII or CurveBuildRegime.Ics;
            // For example, a LICAT build with curves and errors is skipped with "the last build
            // has errors", while an ICS build with curves and errors passes here and gets the
            // partial note below. A build with no curves is skipped in every regime, and its
            // message names errors first when the build has any.
            if (!result.HasCurves || (result.HasErrors && !partialBuild))
            {
                skipped?.Add($"{RegimeLabel(regime)}: {(result.HasErrors ? "the last build has errors" : "the last build has no curves")} ({result.Status}).");
                continue;
            }
            if (result.HasErrors)
            {
                skipped?.Add($"{RegimeLabel(regime)}: the last build has errors, so only the curves it completed are written ({result.Status}).");
            }
            // The source text and valuation date are shared by all rows of the regime; ICS rows
            // may override the date with their own points' AsOfDate.
            var source = SourceText(regime, result);
            var asOf = result.ValuationDate;
            switch (regime)
            {
                case CurveBuildRegime.SolvencyII:
                    // When the stresses are generated from the built Base, only the Base curves are written.
                    var baseOnly = inputs.Source == CurveSource.BuiltBaseGeneratedStresses;
                    // The group key holds the point's Regime (the S2 basis), which is written to
                    // the Basis column. Sorting is by currency, then curve type and scenario in
                    // enum order; the sort is stable, so groups that differ only in basis keep
                    // their first-seen order.
                    rows.AddRange(result.SolvencyIiCurves
                        .Where(p => (p.CurveType is CurveType.RFR or CurveType.RFRVA)
                            && (!baseOnly || p.Scenario == CurveScenario.Base))
                        .GroupBy(p => (p.Regime, Normalize(p.Currency), p.CurveType, p.Scenario))
                        .OrderBy(g => g.Key.Item2, StringComparer.Ordinal)
                        .ThenBy(g => g.Key.Item3)
                        .ThenBy(g => g.Key.Item4)
                        .Select(g => Row(regime, g.Key.Item2, g.Key.Item3.ToString(), g.Key.Item4.ToString(),
                            string.Empty, string.Empty, g.Key.Item1.ToString(), asOf, source,
                            g.Select(p => (p.TenorYears, p.Rate)))));
                    break;

                case CurveBuildRegime.Ics:
                    // A basis that IcsBasis.NormalizeKey does not recognise becomes blank, the ICS
                    // basis itself. Rows are sorted by basis first, and the blank ICS basis comes
                    // before ESR, KICS and TWICS under ordinal order. The date is the first
                    // non-null AsOfDate among the curve's points, falling back to the build's
                    // valuation date.
                    rows.AddRange(result.IcsCurves
                        .GroupBy(p => (Normalize(p.Currency), p.CurveType, p.Bucket, IcsCurveSet.NormalizeId(p.CurveSetId), IcsBasis.NormalizeKey(p.Basis) ?? string.Empty))
                        .OrderBy(g => g.Key.Item5, StringComparer.Ordinal)
                        .ThenBy(g => g.Key.Item1, StringComparer.Ordinal)
                        .ThenBy(g => g.Key.Item4, StringComparer.Ordinal)
                        .ThenBy(g => g.Key.Item3)
                        .ThenBy(g => g.Key.Item2)
                        .Select(g => Row(regime, g.Key.Item1, g.Key.Item2.ToString(), string.Empty, g.Key.Item3.ToString(),
                            g.Key.Item4, g.Key.Item5,
                            g.Select(p => p.AsOfDate).FirstOrDefault(d => d.HasValue) ?? asOf, source,
                            g.Select(p => (p.TenorYears, p.Rate)))));
                    break;

                case CurveBuildRegime.Bermuda:
                    // IndexOf returns the list's length for an unknown scenario, so such a
                    // scenario sorts after the known ones instead of failing.
                    rows.AddRange(result.BermudaCurves
                        .GroupBy(p => (Normalize(p.Currency), BermudaCurveScenarios.Normalize(p.Scenario)))
                        // The scenarios' own order, not alphabetical.
                        .OrderBy(g => g.Key.Item1, StringComparer.Ordinal)
                        .ThenBy(g => IndexOf(BermudaCurveScenarios.All, g.Key.Item2))
                        .Select(g => Row(regime, g.Key.Item1, string.Empty, g.Key.Item2, string.Empty, string.Empty, string.Empty, asOf, source,
                            g.Select(p => (p.TenorYears, p.Rate)))));
                    break;

                default:
                {
                    var name = CurveBuildSelection.RegimeName(regime);
                    // Points tagged with another regime are skipped. Groups whose normalized key
                    // or curve type comes out empty are dropped, so points with an unrecognised
                    // key or type never reach the sheet.
                    rows.AddRange(result.RegimeCurves
                        .Where(p => RegimeCurveRegimes.Normalize(p.Regime) == name)
                        .GroupBy(p => (RegimeCurveSet.NormalizeKey(name, p.Key), RegimeCurveTypes.Normalize(name, p.CurveType)))
                        .Where(g => g.Key.Item1.Length > 0 && g.Key.Item2.Length > 0)
                        .OrderBy(g => g.Key.Item1, StringComparer.Ordinal)
                        .ThenBy(g => IndexOf(RegimeCurveTypes.For(name), g.Key.Item2))
                        .Select(g => Row(regime, g.Key.Item1, g.Key.Item2, string.Empty, string.Empty, string.Empty, string.Empty, asOf, source,
                            g.Select(p => (p.TenorYears, p.Rate)))));
                    break;
                }
            }
        }
        // Drop any row left with no curve points.
        rows.RemoveAll(r => r.Points.Count == 0);
        // Row drops non-finite and non-positive tenors, so a group can end with no nodes; the
        // RemoveAll above ensures each returned row has at least one point.
        return rows;
    }

    /// <summary>
    /// Tenors are rounded to 10 decimals before grouping, so 5 and 5.00000000001 are one node, and
    /// the last rate given for a tenor wins. For example, (1, 0.030), (0, 0.020), (1.0, 0.031) and
    /// (5, NaN) give the single node (1, 0.031). Check uses the same rounding, so a row built here
    /// never fails its "tenor given twice" test. AsOfDate loses its time of day.
    /// </summary>
    private static BuiltCurveRow Row(
        CurveBuildRegime regime, string key, string curveType, string scenario,
        string bucket, string curveSet, string basis, DateTime? asOf, string source,
        IEnumerable<(double Tenor, double Rate)> points) =>
        new()
        {
            Regime    = regime,
            Key       = key,
            CurveType = curveType,
            Scenario  = scenario,
            Bucket    = bucket,
            CurveSet  = curveSet,
            Basis     = basis,
            AsOfDate  = asOf?.Date,
            Source    = source,
            // One node per tenor: the last rate given for it.
            Points    = points
                .Where(p => double.IsFinite(p.Tenor) && p.Tenor > 0 && double.IsFinite(p.Rate))
                .GroupBy(p => Math.Round(p.Tenor, 10))
                .Select(g => new BuiltCurveNode(g.Key, g.Last().Rate))
                .OrderBy(p => p.TenorYears)
                .ToList(),
        };

    /// <summary>
    /// Gives the Source cell text shared by all of a regime's rows.
    /// </summary>
    private static string SourceText(CurveBuildRegime regime, CurveBuildOutcome result)
    {
        var from = result.SourceFile;
        // The build date is formatted with the invariant culture as yyyy-MM-dd, and " from " with
        // the file is added only when SourceFile is non-empty.
        return string.Create(CultureInfo.InvariantCulture,
            $"Curve builder: {RegimeLabel(regime)} built {result.BuiltAtUtc:yyyy-MM-dd}{(from.Length > 0 ? " from " + from : string.Empty)}");
    }

    /// <summary>
    /// The reason a built row cannot be pasted back in, or nothing when it can: a row needs
    /// known names (case-insensitive) for its identifiers, rates that are decimals
    /// (never percents) and at least one tenor above zero, each tenor given once.
    /// </summary>
    public static string Check(BuiltCurveRow row)
    {
        // The checks run in a fixed order, points first and identifiers after, and only the first
        // failure is reported; an empty string means the row is usable.
        System.ArgumentNullException.ThrowIfNull(row);

        // The key is trimmed only for the messages and the LICAT normalization; IsCurrency trims
        // again by itself.
        var key = (row.Key ?? string.Empty).Trim();
        if (row.Points.Count == 0)
        {
            return "it has no rates in the tenor columns";
        }
        if (row.Points.Any(p => !double.IsFinite(p.TenorYears) || p.TenorYears <= 0))
        {
            return "a tenor is not a number of years above zero";
        }
        // Rates must lie strictly between -1 and 1, so 4.5 (a percent) fails while 0.045 passes; a
        // rate of exactly 1 or -1 also fails.
        if (row.Points.Any(p => !double.IsFinite(p.Rate) || p.Rate <= -1 || p.Rate >= 1))
        {
            return "a rate is not a decimal (use 0.045 for 4.5%)";
        }
        // Uses the same 10-decimal rounding as Row, so 2 and 2.00000000001 count as the same tenor
        // given twice.
        if (row.Points.GroupBy(p => Math.Round(p.TenorYears, 10)).Any(g => g.Count() > 1))
        {
            return "a tenor is given twice";
        }
        switch (row.Regime)
        {
            case CurveBuildRegime.SolvencyII:
                // IsCurrency only checks for three letters after trimming and uppercasing, so any
                // such code, listed or not, passes.
                if (!IsCurrency(key))
                {
                    return $"Key '{key}' is not a three-letter currency code";
                }
                // TryCurveType accepts only RFR and RFRVA, even when the text names another
                // CurveType member.
                if (!TryCurveType(row.CurveType, out _))
                {
                    return $"CurveType '{row.CurveType}' is not RFR or RFRVA";
                }
                if (!TryScenario(row.Scenario, out _))
                {
                    return $"Scenario '{row.Scenario}' is not Base, Up or Down";
                }
                // Letters and digits of the cell must name a Regime member, case-insensitively; a
                // blank cell counts as EUPostReform.
                if (!TryBasis(row.Basis, out _))
                {
                    return $"Basis '{row.Basis}' is not {string.Join(" or ", Enum.GetNames<Regime>())}";
                }
                return string.Empty;

            case CurveBuildRegime.Ics:
                if (!IsCurrency(key))
                {
                    return $"Key '{key}' is not a three-letter currency code";
                }
                // The out variable's type selects the enum TryName parses against.
                if (!TryName(row.CurveType, out IcsCurveType _))
                {
                    return $"CurveType '{row.CurveType}' is not an ICS curve type " +
                           $"({string.Join(", ", Enum.GetNames<IcsCurveType>())})";
                }
                // A blank bucket passes as General.
                if (!TryBucket(row.Bucket, out _))
                {
                    return $"Bucket '{row.Bucket}' is not {string.Join(", ", Enum.GetNames<IcsLiabilityBucket>())}";
                }
                // The basis is valid when IcsBasis.NormalizeKey gives a value, which includes
                // blank for the ICS itself; CurveSet is not checked.
                return IcsBasis.NormalizeKey(row.Basis) is not null
                    ? string.Empty
                    : $"Basis '{row.Basis}' is not blank (the ICS) or {string.Join(", ", IcsBasis.Local.Select(b => b.Id))}";

            case CurveBuildRegime.Bermuda:
                if (!IsCurrency(key))
                {
                    return $"Key '{key}' is not a three-letter currency code";
                }
                // Besides the names in BermudaCurveScenarios.All, "Up", "Down" and any text
                // IsStandardApproach accepts pass.
                return TryBermudaScenario(row.Scenario, out _)
                    ? string.Empty
                    : $"Scenario '{row.Scenario}' is not {string.Join(", ", BermudaCurveScenarios.All)}";

            default:
                var name = CurveBuildSelection.RegimeName(row.Regime);
                // LICAT keys are regions; the other regimes' keys are currencies.
                var set = RegimeCurveSet.NormalizeKey(name, key);
                // The normalized key is what is tested: for LICAT it only has to be non-empty, for
                // the other regimes it must also be three letters. The message still shows the raw
                // key.
                if (set.Length == 0 || (name != "LICAT" && !IsCurrency(set)))
                {
                    return name == "LICAT"
                        ? $"Key '{key}' is not a LICAT region ({string.Join(", ", CanadaItemCatalog.Regions)})"
                        : $"Key '{key}' is not a three-letter currency code";
                }
                // A curve type passes when RegimeCurveTypes.Normalize gives a non-empty name for
                // this regime.
                return RegimeCurveTypes.Normalize(name, row.CurveType).Length > 0
                    ? string.Empty
                    : $"CurveType '{row.CurveType}' is not a {RegimeLabel(row.Regime)} curve type " +
                      $"({string.Join(", ", RegimeCurveTypes.For(name))})";
        }
    }

    /// <summary>
    /// The identity of the curve a row supplies — rows with the same identity supply the
    /// same curve, however their identifiers are spelled — or nothing when the row fails
    /// <see cref="Check"/>.
    /// </summary>
    public static string Identity(BuiltCurveRow row)
    {
        // Gives the key that decides which pasted rows supply the same curve.
        System.ArgumentNullException.ThrowIfNull(row);

        // An empty identity stands for an unusable row, so callers can tell "no identity" apart
        // from any real one.
        if (Check(row).Length > 0)
        {
            return string.Empty;
        }
        var regime = RegimeLabel(row.Regime);
        switch (row.Regime)
        {
            case CurveBuildRegime.SolvencyII:
                // These parses cannot fail after Check passed, and their out values are canonical
                // names. For example, Key " eur ", CurveType "rfr", Scenario "base" and a blank
                // Basis give "{label} EUPostReform EUR RFR Base", the same as "EUR", "RFR", "Base"
                // and "EUPostReform".
                TryBasis(row.Basis, out var basis);
                TryCurveType(row.CurveType, out var type);
                TryScenario(row.Scenario, out var scenario);
                return $"{regime} {basis} {Normalize(row.Key)} {type} {scenario}";

            case CurveBuildRegime.Ics:
                TryName(row.CurveType, out IcsCurveType icsType);
                TryBucket(row.Bucket, out var bucket);
                // The curve set and basis parts are added only when non-empty, so an ICS-basis row
                // with no curve set has just regime, currency, type and bucket.
                var set = IcsCurveSet.NormalizeId(row.CurveSet);
                var icsBasis = IcsBasis.NormalizeKey(row.Basis) ?? string.Empty;
                return $"{regime} {Normalize(row.Key)} {icsType} {bucket}" +
                    (set.Length > 0 ? $" (curve set {set})" : string.Empty) +
                    (icsBasis.Length > 0 ? $" (basis {icsBasis})" : string.Empty);

            case CurveBuildRegime.Bermuda:
                // The scenario is the normalized form from TryBermudaScenario, so its aliases give
                // the same identity as the canonical name.
                TryBermudaScenario(row.Scenario, out var bScenario);
                return $"{regime} {Normalize(row.Key)} {bScenario}";

            default:
                var name = CurveBuildSelection.RegimeName(row.Regime);
                // The key and curve type are the regime's normalized forms, the same ones Check
                // required to be non-empty.
                return $"{regime} {RegimeCurveSet.NormalizeKey(name, row.Key)} {RegimeCurveTypes.Normalize(name, row.CurveType)}";
        }
    }

    /// <summary>
    /// Puts the given rows into <paramref name="run"/> as supplied curves: for every regime
    /// the rows carry, the run's curves of the same identity are replaced by the rows.
    /// Rows that fail <see cref="Check"/> are left out.
    /// </summary>
    /// <remarks>
    /// Solvency II rows need the Base curve of their basis, currency and curve type on the
    /// sheet; an Up or Down the sheet does not have is generated from the Base by the
    /// curve generator.
    /// </remarks>
    /// <returns>
    /// Notes about what was replaced and about what is not used (Solvency II rows for a
    /// basis other than the run's, rows without their Base curve, and Up and Down curves
    /// the generator creates again).
    /// </returns>
    public static IReadOnlyList<BuiltCurvesNote> ApplyAsSupplied(RunModel run, IReadOnlyList<BuiltCurveRow> rows)
    {
        System.ArgumentNullException.ThrowIfNull(run);
        System.ArgumentNullException.ThrowIfNull(rows);

        var notes = new List<BuiltCurvesNote>();
        // Rows that fail Check are dropped without a note.
        var usable = rows.Where(r => Check(r).Length == 0).ToList();
        // Regimes are handled in CurveBuildInputs.Regimes order, so a row whose Regime is not in
        // that list is never applied.
        foreach (var regime in CurveBuildInputs.Regimes)
        {
            var ofRegime = usable.Where(r => r.Regime == regime).ToList();
            if (ofRegime.Count == 0)
            {
                continue;
            }
            switch (regime)
            {
                case CurveBuildRegime.SolvencyII:
                    // Solvency II can return several notes; each other regime returns exactly one.
                    notes.AddRange(ApplySolvencyIi(run, ofRegime));
                    break;
                case CurveBuildRegime.Ics:
                    notes.Add(ApplyIcs(run, ofRegime));
                    break;
                case CurveBuildRegime.Bermuda:
                    notes.Add(ApplyBermuda(run, ofRegime));
                    break;
                default:
                    notes.Add(ApplyRegimeCurves(run, regime, ofRegime));
                    break;
            }
        }
        return notes;
    }

    /// <summary>
    /// This is an iterator, so nothing here, including the changes to run.Curves, happens until the
    /// sequence is enumerated; ApplyAsSupplied's AddRange enumerates it at once.
    /// </summary>
    private static IEnumerable<BuiltCurvesNote> ApplySolvencyIi(RunModel run, List<BuiltCurveRow> rows)
    {
        // One row per basis, currency, curve type and scenario: the last one given.
        var curves = rows
            .Select(r =>
            {
                // The parses cannot fail because the rows passed Check; they turn each row's cells
                // into canonical values.
                TryBasis(r.Basis, out var basis);
                TryCurveType(r.CurveType, out var type);
                TryScenario(r.Scenario, out var scenario);
                // Grouping keeps the last whole row of each identity in sheet order; rows of the
                // same identity are not merged node by node.
                return (Basis: basis, Currency: Normalize(r.Key), Type: type, Scenario: scenario, Row: r);
            })
            .GroupBy(x => (x.Basis, x.Currency, x.Type, x.Scenario))
            .Select(g => g.Last())
            .ToList();
        // A basis, currency and curve type is replaced only when the sheet has its Base curve.
        var units = curves
            .Where(x => x.Scenario == CurveScenario.Base)
            .Select(x => (x.Basis, x.Currency, x.Type))
            .ToHashSet();
        // used holds every scenario of a unit that has its Base; withoutBase holds the Up and Down
        // rows whose Base is not on the sheet.
        var used = curves.Where(x => units.Contains((x.Basis, x.Currency, x.Type))).ToList();
        var withoutBase = curves.Where(x => !units.Contains((x.Basis, x.Currency, x.Type))).ToList();

        // Every run curve of a unit is removed, whatever its scenario. Pasting only the EUR RFR
        // Base of a basis therefore also removes the run's EUR RFR Up and Down of that basis.
        run.Curves.RemoveAll(p => units.Contains((p.Regime, Normalize(p.Currency), p.CurveType)));
        foreach (var curve in used)
        {
            foreach (var node in curve.Row.Points)
            {
                // Each node becomes one CurvePoint carrying the row's canonical basis, currency,
                // type and scenario.
                run.Curves.Add(new CurvePoint
                {
                    Regime     = curve.Basis,
                    Currency   = curve.Currency,
                    CurveType  = curve.Type,
                    Scenario   = curve.Scenario,
                    TenorYears = node.TenorYears,
                    Rate       = node.Rate,
                });
            }
        }

        // One note per basis, in Regime enum order.
        foreach (var basis in units.Select(u => u.Basis).Distinct().OrderBy(b => b))
        {
            var ofBasis = used.Where(x => x.Basis == basis).ToList();
            var currencies = string.Join(", ", ofBasis.Select(x => x.Currency).Distinct().OrderBy(c => c, StringComparer.Ordinal));
            var scenarios = string.Join(", ", ofBasis.Select(x => x.Scenario).Distinct().OrderBy(s => s));
            var types = string.Join(", ", ofBasis.Select(x => x.Type).Distinct().OrderBy(t => t));
            // Each unit is counted as three curves: Base, Up and Down. For example, EUR RFR with
            // all three plus a USD RFR Base alone gives 2 × 3 − 4 = 2, so the generation sentence
            // is added.
            var missing = units.Count(u => u.Basis == basis) * 3 - ofBasis.Count;
            yield return new BuiltCurvesNote(CurveBuildRegime.SolvencyII, false,
                $"Solvency II: the pasted {basis} curves ({types}; {scenarios}) of {currencies} replace the S2Curves curves of the same basis, currency and curve type." +
                (missing > 0 ? " An Up or Down the sheet does not have is generated from its Base by the curve generator." : string.Empty),
                "");
            // Curves of a basis other than the run's were still written into run.Curves above;
            // this second note is marked true and says they are not used.
            if (basis != run.Regime)
            {
                yield return new BuiltCurvesNote(CurveBuildRegime.SolvencyII, true,
                    $"Solvency II: the pasted curves are on the {basis} basis, but this workbook calculates Solvency II on the {run.Regime} basis (its Regime setting), so they are not used. Set Regime to {basis} to use them.",
                    $"Set the Solvency II Regime setting to {basis} to use the pasted curves; on {run.Regime} the workbook's own S2Curves curves are used.");
            }
        }

        // These rows were not written, and the run's curves of their basis, currency and type were
        // not removed.
        if (withoutBase.Count > 0)
        {
            yield return new BuiltCurvesNote(CurveBuildRegime.SolvencyII, true,
                "Solvency II: the pasted " + string.Join(", ", withoutBase.Select(x => $"{x.Basis} {x.Currency} {x.Type} {x.Scenario}")) +
                " curve(s) have no Base curve on the sheet, so they are not used; the workbook's own curves of that currency and curve type stay.",
                "Paste the whole BuiltCurves sheet the Curve builder exports: it has the Base curve with its Up and Down.");
        }

        // Only non-Base curves on the run's own basis are counted, since only those would be used
        // and then regenerated.
        var regenerated = used.Where(x => x.Basis == run.Regime && x.Scenario != CurveScenario.Base).ToList();
        // A missing AlvirioInterestShocks setting counts as FALSE, so no note is added.
        if (regenerated.Count > 0 && (run.AlvirioInterestShocks?.GenerateAlways ?? false))
        {
            yield return new BuiltCurvesNote(CurveBuildRegime.SolvencyII, true,
                $"Solvency II: GenerateAlvirioInterestShocks is TRUE, so the curve generator replaces the {regenerated.Count} pasted Up and Down curve(s) with ones generated from the pasted Base curves.",
                "Set GenerateAlvirioInterestShocks to FALSE to use the pasted Up and Down curves, or keep TRUE to generate them.");
        }
    }

    private static BuiltCurvesNote ApplyIcs(RunModel run, List<BuiltCurveRow> rows)
    {
        // Unlike Solvency II, rows of the same identity are merged node by node: for each identity
        // and rounded tenor, the last point wins. A blank Source falls back to a fixed text naming
        // the sheet.
        var points = rows
            .SelectMany(r =>
            {
                TryName(r.CurveType, out IcsCurveType type);
                TryBucket(r.Bucket, out var bucket);
                return r.Points.Select(p => new IcsCurvePoint
                {
                    Currency   = Normalize(r.Key),
                    CurveType  = type,
                    Bucket     = bucket,
                    CurveSetId = IcsCurveSet.NormalizeId(r.CurveSet),
                    TenorYears = p.TenorYears,
                    Rate       = p.Rate,
                    Source     = r.Source.Trim().Length > 0 ? r.Source.Trim() : "Curve builder (BuiltCurves sheet)",
                    AsOfDate   = r.AsOfDate?.Date,
                    Basis      = IcsBasis.NormalizeKey(r.Basis) ?? string.Empty,
                });
            })
            .GroupBy(p => (IcsKey(p), Math.Round(p.TenorYears, 10)))
            .Select(g => g.Last())
            .ToList();

        // covered holds the pasted curve identities. Run points of those identities are dropped, a
        // null IcsCurves counts as empty, and the property gets a new collection instead of being
        // edited in place.
        var covered = points.Select(IcsKey).ToHashSet();
        var kept = (run.IcsCurves ?? new ObservableCollection<IcsCurvePoint>())
            .Where(p => !covered.Contains(IcsKey(p)))
            .ToList();
        run.IcsCurves = new ObservableCollection<IcsCurvePoint>(kept.Concat(points));

        // covered.Count counts curves, not points, for the note.
        var currencies = string.Join(", ", covered.Select(k => k.Currency).Distinct().OrderBy(c => c, StringComparer.Ordinal));
        // Counts the pasted curves of each local basis, and only bases with at least one curve are
        // named.
        var local = IcsBasis.Local
            .Select(b => (Basis: b, Count: covered.Count(k => k.Basis == b.Id)))
            .Where(x => x.Count > 0)
            .Select(x => $"{x.Count} of them {x.Basis.Name} curves, Basis {x.Basis.Id}")
            .ToList();
        return new BuiltCurvesNote(CurveBuildRegime.Ics, false,
            $"ICS: {covered.Count} pasted curve(s) of {currencies} replace the ICSCurves curves of the same currency, curve type, bucket, curve set and basis" +
            (local.Count > 0 ? " (" + string.Join("; ", local) + ")." : "."),
            "");
    }

    /// <summary>
    /// Gives the identity the ICS replacement matches on. A point whose basis NormalizeKey does not
    /// recognise keeps its own basis text in the key, so a run point of such a basis is not taken
    /// to match a pasted curve.
    /// </summary>
    private static (string Currency, IcsCurveType Type, IcsLiabilityBucket Bucket, string CurveSet, string Basis) IcsKey(IcsCurvePoint p) =>
        (Normalize(p.Currency), p.CurveType, p.Bucket, IcsCurveSet.NormalizeId(p.CurveSetId), IcsBasis.NormalizeKey(p.Basis) ?? p.Basis);

    private static BuiltCurvesNote ApplyBermuda(RunModel run, List<BuiltCurveRow> rows)
    {
        // For each currency, scenario and rounded tenor, the last pasted point wins.
        var points = rows
            .SelectMany(r => r.Points.Select(p => new BermudaCurvePoint
            {
                Currency   = Normalize(r.Key),
                Scenario   = BermudaCurveScenarios.Normalize(r.Scenario),
                TenorYears = p.TenorYears,
                Rate       = p.Rate,
                Source     = r.Source.Trim(),
            }))
            .GroupBy(p => (p.Currency, p.Scenario, Math.Round(p.TenorYears, 10)))
            .Select(g => g.Last())
            .ToList();

        // Every scenario of a pasted currency is replaced.
        var currencies = points.Select(p => p.Currency).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Replacement is by currency alone: pasting only EUR Base removes all of the run's EUR
        // curves, InterestUp, InterestDown and StandardApproach included. Other currencies stay,
        // and a null BermudaCurves counts as empty.
        var kept = (run.BermudaCurves ?? new ObservableCollection<BermudaCurvePoint>())
            .Where(p => !currencies.Contains(Normalize(p.Currency)))
            .ToList();
        run.BermudaCurves = new ObservableCollection<BermudaCurvePoint>(kept.Concat(points));

        // Scenarios are listed in BermudaCurveScenarios.All order, with any unknown one last.
        var scenarios = string.Join(", ", points.Select(p => p.Scenario).Distinct().OrderBy(s => IndexOf(BermudaCurveScenarios.All, s)));
        return new BuiltCurvesNote(CurveBuildRegime.Bermuda, false,
            $"Bermuda: the pasted curves ({scenarios}) of {string.Join(", ", currencies.OrderBy(c => c, StringComparer.Ordinal))} replace the BMA curves of the same currency (all four scenarios).",
            "");
    }

    /// <summary>
    /// Applies the remaining regimes' rows to RegimeCurves, which holds several regimes' curves
    /// side by side.
    /// </summary>
    private static BuiltCurvesNote ApplyRegimeCurves(RunModel run, CurveBuildRegime regime, List<BuiltCurveRow> rows)
    {
        var name = CurveBuildSelection.RegimeName(regime);
        // Points are stored under the regime's name with normalized key and curve type, and the
        // last point of each key, type and rounded tenor wins.
        var points = rows
            .SelectMany(r => r.Points.Select(p => new RegimeCurvePoint
            {
                Regime     = name,
                Key        = RegimeCurveSet.NormalizeKey(name, r.Key),
                CurveType  = RegimeCurveTypes.Normalize(name, r.CurveType),
                TenorYears = p.TenorYears,
                Rate       = p.Rate,
                Source     = r.Source.Trim(),
            }))
            .GroupBy(p => (p.Key, p.CurveType, Math.Round(p.TenorYears, 10)))
            .Select(g => g.Last())
            .ToList();

        // Every curve type of a pasted key is replaced.
        var keys = points.Select(p => p.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only this regime's points with a pasted key are removed, every curve type of that key
        // included; other regimes' points are kept untouched.
        var kept = (run.RegimeCurves ?? new ObservableCollection<RegimeCurvePoint>())
            .Where(p => RegimeCurveRegimes.Normalize(p.Regime) != name || !keys.Contains(RegimeCurveSet.NormalizeKey(name, p.Key)))
            .ToList();
        run.RegimeCurves = new ObservableCollection<RegimeCurvePoint>(kept.Concat(points));

        // Curve types are listed in RegimeCurveTypes.For order, with any unknown one last.
        var types = string.Join(", ", points.Select(p => p.CurveType).Distinct().OrderBy(t => IndexOf(RegimeCurveTypes.For(name), t)));
        return new BuiltCurvesNote(regime, false,
            $"{RegimeLabel(regime)}: the pasted curves ({types}) of {string.Join(", ", keys.OrderBy(k => k, StringComparer.Ordinal))} replace the RegimeCurves {name} curves of the same {RegimeCurveRegimes.KeyLabel(name).ToLowerInvariant()}.",
            "");
    }

    /// <summary>
    /// Null becomes empty, so every key built with this is non-null, trimmed and uppercase.
    /// </summary>
    private static string Normalize(string? text) => (text ?? string.Empty).Trim().ToUpperInvariant();

    private static bool IsCurrency(string? text)
    {
        // For example, " usd " passes, while "US1" and "EURO" fail.
        var code = Normalize(text);
        return code.Length == 3 && code.All(char.IsLetter);
    }

    /// <summary>The position of <paramref name="item"/> in <paramref name="list"/> (case-insensitive),
    /// or the list's length when it is not there.</summary>
    private static int IndexOf(IReadOnlyList<string> list, string item)
    {
        // Matching is ordinal and case-insensitive; the first match is returned.
        for (var i = 0; i < list.Count; i++)
        {
            if (string.Equals(list[i], item, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }
        return list.Count;
    }

    private static bool TryName<T>(string? text, out T value) where T : struct, Enum
    {
        // Only the enum's declared names match, case-insensitively after trimming. Numeric text
        // such as "1" fails, which Enum.TryParse would accept.
        var trimmed = (text ?? string.Empty).Trim();
        foreach (var name in Enum.GetNames<T>())
        {
            if (name.Equals(trimmed, StringComparison.OrdinalIgnoreCase))
            {
                // Parsing the matched declared name gives the member whatever the text's casing.
                value = Enum.Parse<T>(name);
                return true;
            }
        }
        // On failure the out value is the enum's default member.
        value = default;
        return false;
    }

    /// <summary>
    /// The pattern binds before &amp;&amp;, so the result is false for a parsed type other than RFR
    /// or RFRVA, but the out value still holds that parsed type.
    /// </summary>
    private static bool TryCurveType(string? text, out CurveType type) =>
        TryName(text, out type) && type is CurveType.RFR or CurveType.RFRVA;

    private static bool TryScenario(string? text, out CurveScenario scenario) => TryName(text, out scenario);

    private static bool TryBermudaScenario(string? text, out string scenario)
    {
        // A blank scenario is never known and returns an empty scenario.
        var trimmed = (text ?? string.Empty).Trim();
        var known = trimmed.Length > 0
            && (BermudaCurveScenarios.All.Contains(trimmed, StringComparer.OrdinalIgnoreCase)
                || trimmed.Equals("Up", StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals("Down", StringComparison.OrdinalIgnoreCase)
                || BermudaCurveScenarios.IsStandardApproach(trimmed));
        // Known aliases such as "Up" and "Down" are stored in BermudaCurveScenarios.Normalize's
        // form, so grouping and identity see one spelling.
        scenario = known ? BermudaCurveScenarios.Normalize(trimmed) : string.Empty;
        return known;
    }

    /// <summary>A blank bucket is the General bucket.</summary>
    private static bool TryBucket(string? text, out IcsLiabilityBucket bucket)
    {
        // Whitespace-only text counts as blank.
        if (string.IsNullOrWhiteSpace(text))
        {
            bucket = IcsLiabilityBucket.General;
            return true;
        }
        return TryName(text, out bucket);
    }

    /// <summary>A blank basis is EUPostReform.</summary>
    private static bool TryBasis(string? text, out Regime basis)
    {
        // Non-alphanumeric characters are stripped first, so "EU Post-Reform" becomes
        // "EUPostReform" and then matches case-insensitively.
        var letters = new string((text ?? string.Empty).Where(char.IsLetterOrDigit).ToArray());
        if (letters.Length == 0)
        {
            basis = Regime.EUPostReform;
            return true;
        }
        return TryName(letters, out basis);
    }
}
