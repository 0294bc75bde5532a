using System.Globalization;

namespace MimeNo.Engine.CurveBuilding.SolvencyIi;

/// <summary>
/// Default EIOPA-BoS-26-479 RFR parameters (from and including 30 January 2027)
/// for solvency_ii runs, and their application to the run inputs under a Data Set ID
/// (e.g. EIOPA_RFR_2027). COP, HKD and TWD are kept as not relevant currencies.
/// </summary>
public static class EiopaRfrParameters
{
    /// <summary>Data Set ID of the RFR parameters with application from and including 30 January 2027</summary>
    public const string DataSet2027 = "EIOPA_RFR_2027";

    /// <summary>Source note of the relevant currencies (EIOPA-BoS-26-479)</summary>
    public const string Source2027 = "EIOPA_RFR_Parameters_2027.xlsx (RFR Technical Documentation EIOPA-BoS-26-479, from 30 January 2027)";

    /// <summary>Source note of the not relevant currencies (COP, HKD, TWD)</summary>
    public const string SourceNotRelevant2027 = "EIOPA_RFR_Parameters_COP_HKD_TWD_2027.xlsx: EIOPA's recommended parameters; not a relevant currency from 30 January 2027";

    /// <summary>
    /// Steady-state alpha: 11% for all currencies, 40% for SEK.
    /// </summary>
    public static double SteadyStateAlpha(string currency) =>
        IsSek(currency) ? 0.40 : 0.11;

    /// <summary>
    /// Illustrative CRA in basis points: 0 for OIS curves, 35 for CNY, COP, HKD and TWD,
    /// 10 otherwise.
    /// </summary>
    public static double IllustrativeCraBps(EiopaCurrencyParameters currency)
    {
        if (currency.Instrument == "OIS")
        {
            return 0;
        }

        // The currency code is compared by exact, case-sensitive match, unlike IsSek, which trims
        // and ignores case.
        return currency.Currency is "CNY" or "COP" or "HKD" or "TWD" ? 35 : 10;
    }

    /// <summary>
    /// Phase-in weights per year (2027-2032) for all currencies and for SEK.
    /// </summary>
    public static IReadOnlyList<(int Year, double WeightCore, double WeightSek)> PhaseIn { get; } =
    [
        (2027, 0.20, 0.70),
        (2028, 0.182, 0.64),
        (2029, 0.164, 0.58),
        (2030, 0.146, 0.52),
        (2031, 0.128, 0.46),
        (2032, 0.11, 0.40),
    ];

    /// <summary>
    /// The currencies of EIOPA-BoS-26-479 with instrument, coupon frequency, FSP, UFR,
    /// DLT tenors and LLFR weights; COP, HKD and TWD are not relevant currencies.
    /// </summary>
    public static IReadOnlyList<EiopaCurrencyParameters> Currencies2027 { get; } =
    [
        // European currencies
        new("EUR", "Euro", "SWP", 1, 20, 0.033, "1-15, 20, 25, 30, 40, 50", [(20, 0.29), (25, 0.07), (30, 0.57), (40, 0.04), (50, 0.03)], 0, true),
        new("CHF", "Swiss franc", "OIS", 1, 10, 0.023, "1, 2, 5, 7, 10", [(10, 1.00)], 0, true),
        new("CZK", "Czech koruna", "SWP", 1, 10, 0.033, "1-3, 5, 10", [(10, 1.00)], 0, true),
        new("DKK", "Danish krone", "SWP", 1, 20, 0.033, "1-15, 20, 25, 30, 40, 50", [(20, 0.29), (25, 0.07), (30, 0.57), (40, 0.04), (50, 0.03)], 1.00, true),
        new("HUF", "Hungarian forint", "GOV", 0, 10, 0.042, "1-10", [(10, 1.00)], 0, true),
        new("ISK", "Icelandic króna", "GOV", 0, 9, 0.033, "1, 2, 4, 9", [(9, 1.00)], 0, true),
        new("NOK", "Norwegian krone", "SWP", 1, 10, 0.033, "1, 2, 5, 10", [(10, 1.00)], 0, true),
        new("PLN", "Polish zloty", "SWP", 1, 10, 0.033, "1-3, 5, 10", [(10, 1.00)], 0, true),
        new("RON", "Romanian leu", "GOV", 0, 10, 0.033, "1-8, 10", [(10, 1.00)], 0, true),
        new("SEK", "Swedish krona", "SWP", 1, 10, 0.033, "1-3, 5, 10", [(10, 1.00)], 0, true),
        // Other currencies
        new("AUD", "Australian dollar", "SWP", 2, 10, 0.033, "1-10, 12, 15, 20, 25, 30", [(10, 0.87), (12, 0.03), (15, 0.04), (20, 0.03), (25, 0.01), (30, 0.02)], 0, true),
        new("CAD", "Canadian dollar", "OIS", 2, 10, 0.033, "1-5, 7, 8, 10, 30", [(10, 0.89), (30, 0.11)], 0, true),
        new("CNY", "Renminbi-yuan", "SWP", 4, 5, 0.0405, "1-5", [(5, 1.00)], 0, true),
        new("GBP", "Pound sterling", "OIS", 1, 30, 0.033, "1-10, 12, 15, 20, 25, 30", [(30, 1.00)], 0, true),
        new("JPY", "Japanese yen", "OIS", 1, 20, 0.032, "1-12, 15, 20, 25, 30", [(20, 0.63), (25, 0.06), (30, 0.31)], 0, true),
        new("USD", "US dollar", "OIS", 1, 20, 0.033, "1-10, 12, 15, 20, 25, 30", [(20, 0.25), (25, 0.05), (30, 0.70)], 0, true),
        new("COP", "Colombian peso", "GOV", 0, 10, 0.042, "1-10", [(10, 1.00)], 0, false),
        new("HKD", "Hong Kong dollar", "SWP", 4, 5, 0.033, "1-3, 5, 10", [(5, 0.90), (10, 0.10)], 0, false),
        new("TWD", "New Taiwan dollar", "GOV", 0, 10, 0.033, "1-10", [(10, 1.00)], 0, false),
    ];

    /// <summary>
    /// Applies the RFR parameters of the given currencies under the Data Set ID. For each
    /// currency the currency parameter, convergence parameter and LLFR component rows of
    /// the same data set and currency are replaced by the currency parameters, the
    /// steady-state alpha (year 0), the phase-in weights per year and the LLFR weights.
    /// Without an explicit source the source note follows the currency's relevance.
    /// </summary>
    public static void Apply(AlvirioCurveData data,
        string dataSetId,
        IEnumerable<EiopaCurrencyParameters> currencies,
        string? source = null)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentException.ThrowIfNullOrWhiteSpace(dataSetId);

        foreach (var currency in currencies)
        {
            // The first three parameters are never read; only the data set and currency strings
            // decide the match, so one predicate serves all three row lists.
            bool SameRows(CurrencyParameterInput x, ConvergenceParameterInput y, LlfrComponentInput z, string set, string curr) =>
                set.Equals(dataSetId, StringComparison.OrdinalIgnoreCase) && curr.Equals(currency.Currency, StringComparison.OrdinalIgnoreCase);

            // Removing the rows of this data set and currency first makes Apply idempotent: a
            // repeated call replaces the rows rather than duplicating them. Rows of other data
            // sets are kept.
            data.CurrencyParameters.RemoveAll(x => SameRows(x, null, null, x.DataSetId, x.Currency));
            data.ConvergenceParameters.RemoveAll(x => SameRows(null, x, null, x.DataSetId, x.Currency));
            data.LlfrComponents.RemoveAll(x => SameRows(null, null, x, x.DataSetId, x.Currency));

            // Currency parameters: UFR, steady-state alpha and instrument data.
            data.CurrencyParameters.Add(new CurrencyParameterInput(
                dataSetId,
                currency.Currency,
                currency.Name,
                currency.FspYears,
                currency.Ufr,
                SteadyStateAlpha(currency.Currency))
            {
                DltTenors = currency.DltTenors,
                Instrument = currency.Instrument,
                CouponFrequency = currency.CouponFrequency,
                CuraBps = currency.CuraBps,
                Source = source ?? (currency.Relevant ? Source2027 : SourceNotRelevant2027)
            });

            // Steady-state convergence parameter (year 0): alpha = 11%, 40% SEK.
            data.ConvergenceParameters.Add(new ConvergenceParameterInput(
                dataSetId,
                currency.Currency,
                0,
                ConvergenceRegime.SteadyState,
                SteadyStateAlpha(currency.Currency)));

            // Phase-in convergence parameters per year (SEK weights for SEK).
            foreach (var (year, weightCore, WeightSek) in PhaseIn)
            {
                // Six phase-in rows per currency, one for each year 2027 to 2032; for SEK the
                // alpha runs from 0.70 down to 0.40, otherwise from 0.20 down to 0.11, ending at
                // the steady-state value.
                data.ConvergenceParameters.Add(new ConvergenceParameterInput(
                    dataSetId,
                    currency.Currency,
                    year,
                    ConvergenceRegime.PhaseIn,
                    IsSek(currency.Currency) ? WeightSek : weightCore));
            }

            // The LLFR weights are copied as listed and are not normalised here; the shown tables
            // each sum to 1.00.
            foreach (var (years, weight) in currency.LlfrWeights)
            {
                data.LlfrComponents.Add(new LlfrComponentInput(dataSetId, currency.Currency, years, weight));
            }
        }
    }

    /// <summary>
    /// Applies the EIOPA representative portfolios to the runs: for EUR runs the Dtar of
    /// the composition of the run's country, and for model-bond runs the currency (and,
    /// for EUR, country) model bonds with positive weight and the portfolio mixes,
    /// replacing those of the same run and scope. Returns one note per changed run.
    /// </summary>
    public static List<string> ApplyPortfolios(AlvirioCurveData data, EiopaRepresentativePortfolios portfolios)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(portfolios);

        var notes = new List<string>();
        foreach (var run in data.Runs)
        {
            // The currency and country are normalised once so the "EUR" test and the note text do
            // not depend on the casing or padding of the run inputs.
            var currency = run.Currency.Trim().ToUpperInvariant();
            var country = run.Country.Trim().ToUpperInvariant();

            // Dtar: only the country-specific composition applies to EUR runs.
            var dtarComposition = currency == "EUR"
                ? portfolios.Compositions.FirstOrDefault(c => c.Scope == ScopeType.Country &&
                   c.Portfolio.Equals(country, StringComparison.OrdinalIgnoreCase))
                : null;
            var applied = new List<string>();
            if (dtarComposition is not null)
            {
                // Dtar is the government plus corporate share of the country composition, rounded
                // to six decimals; for example 0.62 + 0.3 gives 0.92.
                run.Dtar = System.Math.Round(dtarComposition.Government + dtarComposition.Corporate, 6);
                applied.Add($"Dtar {run.Dtar.ToString("0.###", CultureInfo.InvariantCulture)} ({country})");
            }

            // EIOPA portfolio model bonds and mixes only for model-bond runs.
            if (run.RcsMode == RcsMode.ModelBond)
            {
                // The currency scope is always tried; the country scope only when a country
                // composition was found, which only happens for EUR runs.
                var scopes = new List<(ScopeType Scope, string Portfolio)> { (ScopeType.Currency, currency) };
                if (dtarComposition is not null)
                {
                    scopes.Add((ScopeType.Country, country));
                }

                foreach (var (scope, portfolio) in scopes)
                {
                    var bonds = portfolios.Bonds
                        .Where(b => b.Scope == scope && b.Portfolio.Equals(portfolio, StringComparison.OrdinalIgnoreCase) && b.Weight > 0)
                        .ToList();
                    var composition = portfolios.Compositions.FirstOrDefault(c => c.Scope == scope &&
                        c.Portfolio.Equals(portfolio, StringComparison.OrdinalIgnoreCase));
                    // A scope without positive-weight bonds or without a composition is skipped
                    // and leaves that scope's existing model bonds and mixes in place.
                    if (bonds.Count == 0 || composition is null)
                    {
                        continue;
                    }

                    // Existing bonds and mixes of this run and scope are removed only after both
                    // inputs are confirmed, so an incomplete portfolio never empties the run.
                    data.ModelBonds.RemoveAll(b => b.RunId.Equals(run.RunId, StringComparison.OrdinalIgnoreCase) && b.Scope == scope);
                    data.PortfolioMixes.RemoveAll(m => m.RunId.Equals(run.RunId, StringComparison.OrdinalIgnoreCase) && m.Scope == scope);
                    data.PortfolioMixes.Add(new PortfolioMixInput(run.RunId, scope, composition.Government, composition.Corporate));
                    foreach (var bond in bonds)
                    {
                        var corporate = bond.BondType == BondType.Corporate;
                        // Only corporate bonds get a sector and CQS; for government bonds the name
                        // is used as the issuer country instead.
                        var (sector, cqs) = corporate ? CorporateBucket(bond.Name) : (null, null);
                        data.ModelBonds.Add(new ModelBondInput
                        {
                            RunId = run.RunId,
                            Scope = scope,
                            BondType = bond.BondType,
                            Name = bond.Name,
                            Composition = bond.Weight,
                            DurationYears = bond.DurationYears,
                            IssuerCountry = corporate ? null : bond.Name,
                            Sector = sector,
                            Cqs = cqs,
                            FrozenMarketCashFlow = bond.MarketCashFlow,
                            FrozenRfrCashFlow = bond.RfrCashFlow,
                            FrozenRcCashFlow = bond.RcCashFlow
                        });
                    }
                    applied.Add($"{bonds.Count} {(scope == ScopeType.Currency ? "currency" : "country")} model bonds ({portfolio})");
                }
            }

            // Runs with nothing applied produce no note, so the count of notes equals the number
            // of changed runs.
            if (applied.Count > 0)
            {
                notes.Add($"{run.RunId}: {string.Join(", ", applied)}");
            }
        }

        return notes;
    }

    /// <summary>
    /// Derives the sector and CQS from a corporate bond name: a name starting with "Non" maps to
    /// NonFinancial, anything else to Financial. The CQS is the unsigned digits after the last
    /// underscore, for example "NonFin_3" gives (NonFinancial, 3); without digits there, or with an
    /// underscore at position 0, the CQS is null.
    /// </summary>
    public static (string Sector, int? Cqs) CorporateBucket(string? name)
    {
        // A null name is handled as empty, giving (Financial, null).
        var value = (name ?? string.Empty).Trim();
        var underscore = value.LastIndexOf('_');
        int? cqs = underscore > 0 &&
            int.TryParse(value[(underscore + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var parsed)
                ? parsed : null;
        return (value.StartsWith("Non", StringComparison.OrdinalIgnoreCase) ? "NonFinancial" : "Financial", cqs);
    }

    private static bool IsSek(string currency) =>
        currency.Trim().Equals("SEK", StringComparison.OrdinalIgnoreCase);
}

/// <summary>Shared data-set-aware selection for approach-specific input rows.</summary>
internal static class DataSelection
{
    public static T[] ByDataSet<T>(this IEnumerable<T> rows, string dataSetId, Func<T, string> dataSet, Func<T, bool> predicate)
    {
        // The predicate is applied before the data set filter, so the fallback also considers only
        // matching rows.
        var all = rows.Where(predicate).ToArray();
        var selected = all.Where(x => dataSet(x).Equals(dataSetId, StringComparison.OrdinalIgnoreCase)).ToArray();
        // When the requested set has no matching rows, GLOBAL rows are returned instead; when
        // neither has any, the result is empty.
        return selected.Length == 0
            ? all.Where(x => dataSet(x).Equals("GLOBAL", StringComparison.OrdinalIgnoreCase)).ToArray()
            : selected;
    }

    /// <summary>
    /// Reports the Data Set ID that selection used: the requested set when it has
    /// matching rows, otherwise GLOBAL (the fallback used above).
    /// </summary>
    public static string EffectiveDataSet<T>(IEnumerable<T> rows, string dataSetId, Func<T, string> dataSet, Func<T, bool> predicate)
        => rows.Any(x => predicate(x) && dataSet(x).Equals(dataSetId, StringComparison.OrdinalIgnoreCase))
            ? dataSetId : "GLOBAL";
}
