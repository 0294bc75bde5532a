/*
 * Loads the example curve data embedded in the assembly as JSON for Solvency II and ICS, and
 * builds fuller example datasets from it. The base loaders read a manifest resource, deserialize
 * it and stamp a descriptive source path with an empty hash. The example builders call a base
 * loader and then change the returned object in place: the Solvency II builder adds 2027 dataset
 * rows, countries, market points and runs, and the ICS builder adds placeholder currency and
 * process rows. Each call reads the resource again. A small record at the end carries run issues
 * and formats them for display.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using MimeNo.Engine.CurveBuilding.Ics;
using MimeNo.Engine.CurveBuilding.SolvencyIi;

namespace MimeNo.Engine.CurveBuilding;

/// <summary>
/// The example data the workbooks open with: the synthetic EIOPA-Italy-style data for
/// Solvency II and the synthetic data for ICS, both embedded in the assembly.
/// </summary>
public static class CurveBuildDemoData
{
    /// <summary>
    /// Resource names passed to Read; each must match an embedded resource name exactly, or Read
    /// throws.
    /// </summary>
    public const string SolvencyIiResource = "CurveBuilding.Demo.SolvencyIiCurveDemoData.json";
    public const string IcsResource = "CurveBuilding.Demo.IcsCurveDemoData.json";
    public const string SolvencyIiFileName = "SCR_CurveData_SolvencyII_Example.xlsx";
    public const string IcsFileName = "SCR_CurveData_ICS_Example.xlsx";

    /// <summary>
    /// One shared options instance for every deserialization: property names match in any case,
    /// numbers may arrive as quoted strings, and JSON comments are skipped.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        ReadCommentHandling = JsonCommentHandling.Skip,
    };

    /// <summary>
    /// The Solvency II example data: the synthetic EIOPA Italy benchmark, unchanged.
    /// </summary>
    public static AlvirioCurveData SolvencyIi()
    {
        // Deserialize returns null when the resource holds the JSON literal null, and that case is
        // turned into an exception here.
        var data = JsonSerializer.Deserialize<AlvirioCurveData>(Read(SolvencyIiResource), Options)
            ?? throw new InvalidOperationException("The Solvency II example curve data could not be read.");
        data.SourcePath = "Example curve data (Solvency II, EIOPA Italy benchmark)";
        // The data comes from the assembly rather than from a file, so there is no file hash to
        // record.
        data.SourceSha256 = string.Empty;
        return data;
    }

    /// <summary>
    /// The full Solvency II example: the synthetic data plus EIOPA's 2027 curve parameters
    /// for every currency, Colombia and Taiwan as countries of the 2027 dataset, and one
    /// risk-free run per currency ahead of the synthetic runs. The euro run applies the
    /// macro volatility adjustment with the RCS of the FULL-MODEL-DEMO run.
    /// </summary>
    public static AlvirioCurveData SolvencyIiExample()
    {
        var data = SolvencyIi();
        data.SourcePath =
            "Example curve data (Solvency II: EIOPA's 2027 parameters for every currency, and the EIOPA Italy benchmark)";
        // This must run before the loops below. The run loop calls First for every Currencies2027
        // currency and throws if no EIOPA_RFR_2027 currency row exists for it.
        EiopaRfrParameters.Apply(data, "EIOPA_RFR_2027", EiopaRfrParameters.Currencies2027, null);
        // The 2026 VA dataset's country parameters carry forward to the 2027 dataset.
        foreach (var parameters in data.CountryParameters
                     .Where(p => p.DataSetId == "EIOPA_RFR_VA_2026").ToList())
            data.CountryParameters.Add(parameters with { DataSetId = "EIOPA_RFR_2027" });
        // Colombia and Taiwan join the 2027 dataset unless it already has them.
        foreach (var (country, name, currency) in new[]
                 {
                     ("CO", "Colombia", "COP"),
                     ("TW", "Taiwan", "TWD"),
                 })
        {
            // Skips countries that are already present, including any that came across from the
            // 2026 copy above, so no country is listed twice in the 2027 dataset.
            if (data.CountryParameters.Any(p => p.DataSetId == "EIOPA_RFR_2027" && p.Country == country))
                continue;
            data.CountryParameters.Add(new CountryParameterInput(
                "EIOPA_RFR_2027", country, name, currency, false, false, null, false));
        }

        // For every 2027 currency, the 2026 market inputs give the market curve up to the
        // FSP and carry forward as the 2027 LLFR inputs.
        foreach (var parameters in data.CurrencyParameters
                     .Where(p => p.DataSetId == "EIOPA_RFR_2027").ToList())
        {
            // Sorted by maturity, so both the market points and the copied LLFR inputs are added
            // in ascending maturity order.
            var market = data.LlfrMarketInputs
                .Where(p => p.DataSetId == "EIOPA_RFR_VA_2026" && p.Currency == parameters.Currency)
                .OrderBy(p => p.MaturityYears)
                .ToList();
            // A currency with no 2026 market inputs gets neither market points nor LLFR inputs.
            if (market.Count == 0)
                continue;
            // Only maturities up to and including the FSP become market points. For example, with
            // an FSP of 20 the 25 and 30 year inputs are left out here.
            data.MarketCurves.AddRange(market
                .Where(p => p.MaturityYears <= parameters.FspYears)
                .Select(p => new MarketCurvePoint("EIOPA_RFR_2027", p.Currency,
                    p.MaturityYears, p.BasicZeroRate)));
            // Every maturity is copied, including those beyond the FSP.
            data.LlfrMarketInputs.AddRange(market.Select(p => p with { DataSetId = "EIOPA_RFR_2027" }));
        }

        // The first run in the loaded data supplies the valuation date, maximum maturity, shock
        // dataset and UFR stress for the new runs. This throws if there are no runs.
        var italy = data.Runs[0];
        // Maps each currency to the country whose volatility adjustment applies. Currencies not
        // listed fall back to the first two letters of the code, so BGN maps to BG. GBP maps to
        // UK, not GB.
        var italyVaCurrencies = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["EUR"] = "IT", ["CZK"] = "CZ", ["DKK"] = "DK", ["HUF"] = "HU", ["ISK"] = "IS",
            ["CHF"] = "CH", ["NOK"] = "NO", ["PLN"] = "PL", ["RON"] = "RO", ["SEK"] = "SE",
            ["GBP"] = "UK", ["AUD"] = "AU", ["CAD"] = "CA", ["CNY"] = "CN", ["COP"] = "CO",
            ["HKD"] = "HK", ["JPY"] = "JP",
            ["TWD"] = "TW", ["USD"] = "US",
        };
        var fullModel = data.FindRun("FULL-MODEL-DEMO");
        var extraRuns = new List<AlvirioCurveSettings>();
        // One run is built for each currency, in the order given by Currencies2027.
        foreach (var currency in EiopaRfrParameters.Currencies2027.Select(c => c.Currency))
        {
            var parameters = data.CurrencyParameters.First(p =>
                p.DataSetId == "EIOPA_RFR_2027" && p.Currency == currency);
            // Every run starts with VA and macro VA switched off and zero published RCS, and takes
            // its FSP, UFR and alpha from that currency's 2027 parameters.
            extraRuns.Add(new AlvirioCurveSettings
            {
                RunId = "RFR-" + currency,
                ValuationDate = italy.ValuationDate,
                Currency = currency,
                Country = italyVaCurrencies.GetValueOrDefault(currency, currency[..2]),
                RcsMode = RcsMode.Published,
                CssrMode = CssrMode.Direct,
                DirectCssr = 1.0,
                UseUSA = false,
                UseMacroVA = false,
                ApplyVA = false,
                PublishedCurrencyRcs = 0.0,
                PublishedCountryRcs = 0.0,
                RoundingMode = VaRoundingMode.IntegerBasisPoints,
                CurveParameterMode = CurveParameterMode.Derived,
                CurveDataSetId = "EIOPA_RFR_2027",
                RcsCurveDataSetId = "EIOPA_RFR_2027",
                ApplicationYear = 2027,
                ConvergenceRegime = ConvergenceRegime.SteadyState,
                MaxMaturityYears = italy.MaxMaturityYears,
                FspYears = parameters.FspYears,
                UfrDiscrete = parameters.UfrDiscrete,
                Alpha = parameters.SteadyStateAlpha,
                CalculateRegulatoryIrShocks = true,
                IrShockDataSetId = italy.IrShockDataSetId,
                UfrStressBps = italy.UfrStressBps,
                RcsDataSetId = "GLOBAL",
                FiMarketValueMode = FiMarketValueMode.DerivedProxy,
            });
        }
        // The euro runs are changed after they are built. They switch on VA and macro VA and take
        // their published RCS from the FULL-MODEL-DEMO run.
        foreach (var extra in extraRuns)
            if (extra.Currency == "EUR")
            {
                extra.ApplyVA = true;
                extra.PublishedCurrencyRcs = fullModel.PublishedCurrencyRcs;
                extra.PublishedCountryRcs = fullModel.PublishedCountryRcs;
                extra.UseMacroVA = true;
                extra.Dtar = 0.656;
            }

        // The new runs go ahead of the synthetic runs. After this, Runs[0] is the first currency's
        // run, not the Italy run.
        data.Runs = extraRuns.Concat(data.Runs).ToList();
        return data;
    }

    /// <summary>The synthetic ICS example data.</summary>
    public static IcsCurveData Ics()
    {
        var data = IcsCurveData.FromJson(Read(IcsResource));
        data.SourcePath = "Example curve data (ICS synthetic example)";
        data.SourceSha256 = string.Empty;
        return data;
    }

    /// <summary>
    /// The ICS example: the synthetic data plus placeholder area 1 and area 2 currencies
    /// the data lacks, each with a copy of the synthetic EUR process row.
    /// </summary>
    public static IcsCurveData IcsExample()
    {
        // Works on the freshly loaded ICS data, adding to its currencies and process tables in
        // place.
        var data = Ics();
        data.SourcePath = "Example curve data (ICS synthetic example and the area 1 and 2 currencies)";
        var currencies = data.Tables["currencies"];
        var process = data.Tables["process"];
        // Every placeholder process row is a copy of this row. First throws if the process table
        // has no EUR row.
        var sample = process.First(p => p.S("currency", "") == "EUR");
        foreach (var (currency, area, lot) in new[]
                 {
                     ("AUD", 1, 30), ("CAD", 1, 30), ("CHF", 1, 10), ("CZK", 1, 15), ("DKK", 1, 20),
                     ("GBP", 1, 50), ("JPY", 1, 30), ("NOK", 1, 10), ("NZD", 1, 20), ("SEK", 1, 10), ("SGD", 1, 20),
                     ("HKD", 2, 15), ("ILS", 2, 20), ("KRW", 2, 20), ("TWD", 2, 10),
                 })
        {
            // Currencies the data already lists are skipped entirely, so they also get no extra
            // process row.
            if (currencies.Any(c => c.S("currency", "") == currency))
                continue;
            // The LTFR is the anchor plus 0.02: area 1 gives 0.038 and area 2 gives 0.044.
            // Math.Round to 6 places removes floating-point noise from the sum.
            var anchor = area == 1 ? 0.018 : 0.024;
            // The source text uses the invariant culture, so the anchor always renders as, for
            // example, 1.8%, whatever the host locale.
            currencies.Add(ModelRow.Of(
                ("currency", currency),
                ("referenceType", "Swap"),
                ("lot", (double)lot),
                ("ltfrMode", "Approved"),
                ("ltfr", Math.Round(anchor + 0.02, 6)),
                ("area", (double)area),
                ("instrumentRiskFree", false),
                ("craBps", 10d),
                ("spreadBucket", currency),
                ("source", string.Create(CultureInfo.InvariantCulture, $"Placeholder — confirm: area {area} LTFR ({anchor:0.0%} expected real rate + 2.0% inflation target), LOT {lot}Y, swap reference with the 10 bp CRA; not official IAIS data"))));
            // A copy of the synthetic process's EUR row.
            var row = sample.Copy();
            // Only the currency and source change. Every other value in the row stays as in the
            // EUR sample.
            row["currency"] = currency;
            row["source"] = "Placeholder — confirm: the synthetic EUR interest-rate process; not official IAIS data";
            process.Add(row);
        }

        return data;
    }

    /// <summary>
    /// Returns the raw embedded JSON text without parsing it.
    /// </summary>
    public static string SolvencyIiJson() => Read(SolvencyIiResource);
    public static string IcsJson() => Read(IcsResource);

    private static string Read(string resource)
    {
        // Looks the resource up by its exact manifest name. A missing resource throws with the
        // name in the message instead of returning null.
        using var stream = typeof(CurveBuildDemoData).Assembly.GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException($"The example curve data '{resource}' is not part of this build.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}

/// <summary>A problem a curve run found, beyond its validation failures.</summary>
public sealed record CurveBuildIssue(
    CurveBuildSeverity Severity,
    string Code,
    string Message,
    string Location = "",
    string RunId = "")
{
    /// <summary>
    /// Only the Error severity counts as an error here.
    /// </summary>
    public bool IsError => Severity == CurveBuildSeverity.Error;

    /// <summary>
    /// Formats the issue as, for example, "Warning C01 (Sheet1!B2): text". The parentheses are
    /// dropped when Location is empty, and RunId is not included.
    /// </summary>
    public override string ToString() =>
        $"{Severity} {Code}{(Location.Length == 0 ? string.Empty : $" ({Location})")}: {Message}";
}
