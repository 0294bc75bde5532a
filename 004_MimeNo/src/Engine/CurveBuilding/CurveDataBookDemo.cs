using MimeNo.Engine.CurveBuilding.Ics;
using MimeNo.Engine.CurveBuilding.Regulatory;
using MimeNo.Engine.CurveBuilding.SolvencyIi;

namespace MimeNo.Engine.CurveBuilding;

/// <summary>
/// The example data book: the Regulatory, Solvency II and ICS example curve
/// data folded together, so one data-source option displays and fits
/// everything. It is built from the existing example files rather than stored
/// as a workbook of its own.
///
/// <para>The market curves are not copied per regime. A currency has one swap
/// curve, so the per-benchmark EIOPA extracts are derived (the Basic Zero Rate
/// plus a 10 bp credit risk adjustment) into the Market curves of the
/// regulatory example, and every regime links to them — the risk-corrected
/// spread benchmark to its own swap curve. A Solvency II currency whose swap
/// curve the book does not hold stays waiting, listed as a curve without
/// rates.</para>
/// </summary>
public static class CurveDataBookDemo
{
    public const double CraBps = 10.0;
    public const string BenchmarkDataSet = "EIOPA_RFR_VA_2026";
    public const string SwapSource = "Illustrative: the EIOPA benchmark's market inputs (May 2026) plus a 10 bp credit risk adjustment";
    public const string RcsDataSet = "EIOPA_ITALY_RCS_2026";
    public const string RcsSource = "Illustrative: the EIOPA Italy benchmark's risk-corrected spread data set (its market zeros) plus a 10 bp credit risk adjustment";

    /// <summary>The swap curve id the data book gives a currency. The
    /// risk-corrected spread data set's own swap curves are kept under
    /// "_SWAP_RCS" instead (see <see cref="RcsCurveId"/>).</summary>
    public static string SwapCurveId(string currency) => $"{currency.Trim().ToUpperInvariant()}_SWAP";

    /// <summary>The risk-corrected spread data set's swap curve id for a
    /// currency. Distinct from the ordinary "{CCY}_SWAP", which stays the
    /// EIOPA-derived swap curve the other links use.</summary>
    public static string RcsCurveId(string currency) => $"{currency.Trim().ToUpperInvariant()}_SWAP_RCS";

    /// <summary>Builds the example data book. The example curve files may
    /// change between builds, so the book is rebuilt from them rather than
    /// stored here.</summary>
    public static CurveDataBook Create()
    {
        var regulatory = RegulatoryCurveDemoData.Create();
        var solvencyII = CurveBuildDemoData.SolvencyIiExample();
        var ics = CurveBuildDemoData.IcsExample();

        // Build data for the benchmarks' swap curves.
        double cra = CraBps / 10_000.0;
        // Keys are trimmed and upper-cased, and each currency's points are sorted by maturity.
        // Every lookup against this dictionary has to normalise the currency the same way.
        var eiopa = solvencyII.LlfrMarketInputs.Where(p => p.DataSetId.Equals(
                BenchmarkDataSet, StringComparison.OrdinalIgnoreCase))
            .GroupBy(p => p.Currency.Trim().ToUpperInvariant())
            .ToDictionary(g => g.Key, g => g.OrderBy(p => p.MaturityYears).ToList(), StringComparer.Ordinal);

        // The extracts replace the benchmark currencies' existing swap curves
        // and go where the first swap curve stood; the other curves stay in
        // place.
        int extractStart = regulatory.MarketCurves.FindIndex(q => q.CurveId.EndsWith(
            "_SWAP", StringComparison.OrdinalIgnoreCase));
        // ToList takes a snapshot first, because removing items while Where is still enumerating
        // MarketCurves would throw. Only ids matching SwapCurveId are removed, so "_SWAP_RCS" and
        // other families stay.
        foreach (var stale in regulatory.MarketCurves.Where(q => eiopa.ContainsKey(
                     q.Currency.Trim().ToUpperInvariant())
                 && q.CurveId.Equals(SwapCurveId(q.Currency), StringComparison.OrdinalIgnoreCase))
                     .ToList())
            regulatory.MarketCurves.Remove(stale);

        var curated = new[] { "USD", "GBP", "EUR", "CAD", "JPY", "CHF", "AUD" };
        // The curated currencies come first, in this fixed order, then any other benchmark
        // currencies in ordinal order. This keeps the row order stable whatever order the input
        // arrives in.
        var extract = curated.Where(eiopa.ContainsKey)
            .Concat(eiopa.Keys.Where(c => !curated.Contains(c)).OrderBy(c => c, StringComparer.Ordinal))
            .SelectMany(currency => eiopa[currency].Select(p => new RegMarketQuote
            {
                CurveId = SwapCurveId(currency),
                Currency = currency,
                Instrument = "Swap",
                QuoteType = "ZeroAnnual",
                MaturityYears = p.MaturityYears,
                Rate = p.BasicZeroRate + cra,
                Source = SwapSource,
            })).ToList();

        // The risk-corrected spread data set's own curves, alongside EIOPA's.
        // Other links use the ordinary swap curve above (see RcsCurveId).
        var regulatoryCurves = solvencyII.MarketCurves
            .Where(p => p.DataSetId.Equals(RcsDataSet, StringComparison.OrdinalIgnoreCase))
            .GroupBy(p => p.Currency.Trim().ToUpperInvariant())
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .SelectMany(g => g.OrderBy(p => p.MaturityYears).Select(p => new RegMarketQuote
            {
                CurveId = RcsCurveId(g.Key),
                Currency = g.Key,
                Instrument = "Swap",
                QuoteType = "ZeroAnnual",
                MaturityYears = p.MaturityYears,
                Rate = p.BasicZeroRate + cra,
                Source = RcsSource,
            })).ToList();
        // An empty list makes extractStart -1, so the new curves are appended; otherwise they go
        // where the first "_SWAP" curve stood. That index was taken before the stale curves were
        // removed, so Math.Min keeps it within range when the removals shorten the list.
        regulatory.MarketCurves.InsertRange(
            extractStart < 0 ? regulatory.MarketCurves.Count : Math.Min(extractStart, regulatory.MarketCurves.Count),
            extract.Concat(regulatoryCurves));

        // Currencies whose benchmark curves are the risk-corrected spread data
        // set's — those links point at the "_SWAP_RCS" families built above,
        // every other benchmark's at the ordinary swap curves.
        var rcsCurrencies = regulatoryCurves.Select(q => q.Currency).ToHashSet(StringComparer.Ordinal);

        // Solvency II currencies whose swap curve the book does not hold stay
        // waiting, listed as curves without rates.
        var waiting = new List<string>();
        foreach (var currency in solvencyII.CurrencyParameters.Select(p => p.Currency.Trim().ToUpperInvariant()).Distinct())
        {
            string id = SwapCurveId(currency);
            // This check runs after InsertRange, so a currency with a freshly derived extract is
            // not listed as waiting. Case is ignored to match how curve ids are compared
            // elsewhere.
            if (!regulatory.MarketCurves.Any(q => q.CurveId.Equals(id, StringComparison.OrdinalIgnoreCase))
                && !waiting.Contains(id))
                waiting.Add(id);
        }

        // Distinct ignores case, so an id already in CurvesWithoutRates in another casing is not
        // added twice.
        regulatory.CurvesWithoutRates = regulatory.CurvesWithoutRates
            .Concat(waiting).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        var alvirioMarket = solvencyII.CurrencyParameters
            .Select(p => (p.DataSetId, Cur: p.Currency.Trim().ToUpperInvariant()))
            .Distinct()
            .Select(x =>
            {
                // Only the "EIOPA_RFR_2027" data set takes per-currency parameters. FirstOrDefault
                // gives null for a currency missing from Currencies2027, and that falls back to
                // the 10 bp default.
                var illustrative = x.DataSetId.Equals("EIOPA_RFR_2027", StringComparison.OrdinalIgnoreCase)
                    ? EiopaRfrParameters.Currencies2027.FirstOrDefault(c => c.Currency == x.Cur)
                    : null;
                bool rcs = x.DataSetId.Equals(RcsDataSet, StringComparison.OrdinalIgnoreCase)
                           && rcsCurrencies.Contains(x.Cur);
                // The "_SWAP_RCS" curve is used only when the data set is the risk-corrected one
                // and that currency has rates. Otherwise it falls back to the ordinary swap curve.
                // An illustrative DKK links to the euro swap curve, because the krone has no curve
                // of its own here.
                string id = rcs
                    ? RcsCurveId(x.Cur)
                    : illustrative?.Currency == "DKK"
                        ? SwapCurveId("EUR")
                        : SwapCurveId(x.Cur);
                return new AlvirioMarketLink
                {
                    DataSetId = x.DataSetId, Currency = x.Cur, MarketCurveId = id,
                    CraBps = illustrative is null ? CraBps : EiopaRfrParameters.IllustrativeCraBps(illustrative),
                    Source = waiting.Contains(id, StringComparer.OrdinalIgnoreCase)
                        ? "No market data in the example: enter the swap curve on MarketCurves"
                        : rcs
                            ? "The risk-corrected spread data set's own swap curve, less the credit risk adjustment"
                            : illustrative is null
                                ? "Swap curve less the credit risk adjustment (EIOPA: 10 bp)"
                                : illustrative.Instrument == "OIS"
                                    ? "Overnight indexed swaps: no credit risk adjustment"
                                    : illustrative.Currency == "DKK"
                                        ? "The euro swap curve less the euro's credit risk adjustment and the krone's currency risk adjustment (1 bp)"
                                        : "Swap curve less the credit risk adjustment (illustrative; EIOPA publishes it monthly)",
                };
            })
            .ToList();

        // The data sets' market inputs are now the swap curves above, so the
        // per-curve market inputs are not carried.
        solvencyII.MarketCurves.Clear();
        solvencyII.LlfrMarketInputs.Clear();
        solvencyII.SourcePath = DataBookSource;

        // ICS: the market sheet is emptied and the euro names the swap curve
        // as its reference, which the data book now holds.
        ics.Tables["market"] = new List<ModelRow>();
        foreach (var currency in ics.Rows("currencies").Where(c => c.S("currency", "")
                     .Equals("EUR", StringComparison.OrdinalIgnoreCase)))
        {
            currency["referenceType"] = "Swap";
            currency["instrumentRiskFree"] = false;
            currency["craBps"] = CraBps;
        }
        var icsMarket = new List<IcsMarketLink>
        {
            // EUR is a swap link; USD is linked to its government curve.
            new() { Currency = "EUR", MarketCurveId = SwapCurveId("EUR"),
                Source = "Swap reference: the swap curve, less the CRA of ICS_Currencies" },
            new() { Currency = "USD", MarketCurveId = "USD_UST",
                Source = "Government reference: the US Treasury curve" },
        };
        foreach (var row in ics.Rows("currencies"))
        {
            string currency = row.S("currency", "").Trim().ToUpperInvariant();
            // Currencies already linked above are skipped, and so are rows with a blank currency.
            // Each other currency gets a link with no MarketCurveId.
            if (currency.Length > 0 && !icsMarket.Any(l => l.Currency == currency))
                icsMarket.Add(new IcsMarketLink
                {
                    Currency = currency,
                    Source = "Placeholder controls: confirm ICS_Currencies, then name the currency's curve here",
                });
        }
        ics.SourcePath = DataBookSource;

        // The Bermuda tab's method applied to the example swap curve.
        foreach (var bermuda in regulatory.Bermuda.Where(b => eiopa.ContainsKey(
                     b.Currency.Trim().ToUpperInvariant())))
        {
            // The government curve is blanked only for benchmark currencies, so their Bermuda
            // entries use the example swap curve instead.
            bermuda.GovernmentCurveId = string.Empty;
            bermuda.Source = "Illustrative: the BMA's method on the example swap curve (the EIOPA benchmark's market inputs plus 10 bp)";
        }

        regulatory.Name = DataBookSource;
        regulatory.SourcePath = DataBookSource;

        var outcome = new CurveDataBook
        {
            Name = "Example curve data: every regime, each market curve entered once",
            Mode = "Illustrative",
            ValuationDate = RegulatoryCurveDemoData.ValuationDate,
            SourcePath = DataBookSource,
            Shared = regulatory,
            SolvencyIi = solvencyII,
            SolvencyIiMarket = alvirioMarket,
            Ics = ics,
            IcsMarket = icsMarket,
        };
        return outcome;
    }

    private const string DataBookSource = "Example curve data (every regime)";
}
